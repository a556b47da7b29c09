/*
 * Spell effect that checks its caster, fixes the parameters, and then runs a small state machine
 * driven from LateUpdate. It waits until OnContinueEffect, spends one preroll frame placing itself
 * at an offset from the caster and snapping to the ground, spawns the fire ring group with the
 * parameters, and then stays active until that group is gone. On the way out it tells the caster
 * the effect ended and destroys itself; an interrupt is first passed on to the ring group.
 */
using System;
using UnityEngine;
using System.Linq;

[AddComponentMenu("")]
public class RingOfFire : SpellEffectRMFX {

	// Inner Data Structures ---

	public const float CANONICAL_RADIUS = 11.63f;

	delegate void UpdateDelegate();

	[Serializable]
	public class ROF_Parameters {
		public float 				ringRadius = CANONICAL_RADIUS;
		public float				ringDuration = 10.6f;
		/// <summary>
		/// Offset in the caster's local space; Update_Preroll turns it into a world position.
		/// </summary>
		public Vector3				ringCenterOffset = new Vector3(0.3f, -0.02f, 0.75f);
		public bool					planarZodiacs = false;
		public bool					projectorZodiacs = true;
		public bool					lights = true;
		[NonSerialized] public ROF_FireCluster fireClusterPrefab = null;
		[NonSerialized] public NamedEffectRMFX burnEffectPrefab = null;
		[NonSerialized] public GameObject	spellCaster;
		// This is now only set in Update_Preroll()
		[NonSerialized] public Vector3		groundNormal = Vector3.zero;
	}
	public ROF_Parameters		spellParameters;
	
	[Serializable]
	public class ROF_ChildEffects
	{
		public ROF_FireRingBase		fireRingPrefab = null;
		public ROF_FireCluster		fireClusterPrefab = null;
		public NamedEffectRMFX		burnEffectPrefab = null;
		public bool					hideChildEffects = false;
	}
	public ROF_ChildEffects		childEffects;
	
	public RMFXCore.GroundConformData	groundConform;
	
	/// <summary>
	/// The current state's update. LateUpdate calls it every frame, so it must be set before the
	/// first LateUpdate.
	/// </summary>
	UpdateDelegate 		updateDelegate;
	EffectResponderImplantRMFX	spellCaster;
	ROF_FireRingBase	liveFireRingGroup = null;
	
	//--------------------------------------
	// Update Delegates
	//--------------------------------------

	protected override void Start()
	{
		base.Start();

		// Do not spawn a ring of fire without a valid spell caster.
		spellCaster = ResolveSpellCaster();
		if(spellCaster == null)
		{
			// The delegate is set before the object is destroyed, so any LateUpdate that still
			// runs has a no-op state to call.
			updateDelegate = new UpdateDelegate(Update_WaitForContinue);
			Destroy (this.gameObject);
			return;
		}

		// The caster and prefab references are filled in after ResolveSpellCaster, so the
		// responder's ModifyEffectParameters sees them unset.
		spellParameters.spellCaster = effectSource; 
		spellParameters.fireClusterPrefab = childEffects.fireClusterPrefab;
		spellParameters.burnEffectPrefab = childEffects.burnEffectPrefab;

		// The clamps run after the responder's changes, so caster modifiers can't push the values
		// past the limits.
		SanitizeParameters();
		
		// A layer mask of 0 hits nothing, so it is replaced with the walkable layers.
		if(groundConform.raycastLayerMask == 0)
		{
			groundConform.raycastLayerMask = RMFXCore.GetWalkableLayerMask();
		}

		// Initialize the update delegate now to prevent the effect from running at full strength for one frame.
		spellCaster.OnBeginEffect(effectName, effectTarget, gameObject);
		// If the responder already called OnContinueEffect during OnBeginEffect, the delegate is
		// Update_Preroll and is kept; otherwise the effect waits.
		if(updateDelegate == null)
		{
			updateDelegate = new UpdateDelegate(Update_WaitForContinue);
		}
	}
	
	protected override void LateUpdate()
	{
		updateDelegate();
	}
	
	public void OnContinueEffect()
	{
		// Preroll runs on the next LateUpdate and then moves on to Update_Active by itself.
		updateDelegate = new UpdateDelegate(Update_Preroll);
	}
	
	public override void OnInterruptEffect()
	{
		if(liveFireRingGroup != null)
		{
			// DontRequireReceiver lets ring children without an OnInterruptEffect handler ignore
			// the message.
			liveFireRingGroup.BroadcastMessage("OnInterruptEffect", SendMessageOptions.DontRequireReceiver);
		}
		Destroy(gameObject);
	}
	
	// Update loop skeletons for each state.

	void Update_WaitForContinue()
	{}
	
	void Update_Preroll()
	{
		// Parenting briefly to the caster turns the local offset into a world position and
		// rotation; unparenting leaves the ring fixed in the world there.
		transform.parent = effectSource.transform;
		transform.localPosition = spellParameters.ringCenterOffset;
		transform.localRotation = Quaternion.identity;
		transform.parent = null;
		
		Vector3 up, normal;
		// The ground point becomes the ring group's spawn position, and the normal is handed on to
		// the clusters and zodiacs.
		RMFXCore.ConformToGround(groundConform, transform.position, out up, out normal);
		spellParameters.groundNormal = normal;
		
		// The ring spawns at the ground point with the rotation the preroll took from the caster.
		liveFireRingGroup = Instantiate(childEffects.fireRingPrefab, up, transform.rotation) as ROF_FireRingBase;
		if(liveFireRingGroup != null)
		{
			liveFireRingGroup.InitEffectGroupInstance(this, "ROF FireRing FX", childEffects.hideChildEffects);
			liveFireRingGroup.SetParameters(spellParameters);
		}
		
		updateDelegate = new UpdateDelegate(Update_Active);
	}

	void Update_Active()
	{
		// Unity's null check is true once the group has been destroyed, for example by its own
		// children finishing, and this ends the spell.
		if (liveFireRingGroup == null)
		{
			spellCaster.OnEndEffect(effectName, gameObject);
			Destroy(gameObject);
		}
	}
		
	//--------------------------------------
	// Support Stuff
	//--------------------------------------
	
	EffectResponderImplantRMFX ResolveSpellCaster()
	{
		EffectResponderImplantRMFX responder = null;
		if(effectSource != null)
		{
			responder = effectSource.GetComponent<EffectResponderImplantRMFX>();
		}
		if(responder == null)
		{
			Debug.LogWarning(GetType().Name + ": Cannot cast, spellCaster is missing. => " + name);
			return null;
		}
		// The responder can refuse this effect for this target, and the spell is then not cast.
		if(!responder.IsValidEffectResponder(effectName, effectTarget, gameObject))
		{
			Debug.LogWarning(GetType().Name + ": Cannot cast, spellCaster is invalid for this spell. => " + name);
			return null;
		}
		
		// Transmit our modifications.
		responder.ModifyEffectParameters(effectName, spellParameters);
		return responder;
	}

	void SanitizeParameters()
	{
		// The lowest duration is 3.3 s. This keeps the crackle loop's length (duration − 2.2) at
		// 1.1 s or more and the flames' length (duration − 2.6) positive. The radius is held
		// between 2 and 50.
		if(spellParameters.ringDuration < (2.2f + 1.1f)) spellParameters.ringDuration = 2.2f + 1.1f;
		if(spellParameters.ringRadius < 2.0f) spellParameters.ringRadius = 2.0f;
		if(spellParameters.ringRadius > 50.0f) spellParameters.ringRadius = 50.0f;
	}
}
