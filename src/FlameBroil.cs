/*
 * Fireball spell run as a state machine stepped in LateUpdate. Start checks caster, target and
 * prefabs, or destroys itself. It then waits for OnContinueEffect, spawns the conjuring and
 * optional fire ring groups on the ground normal, and goes active. The caster's ACTION event bit
 * ignites the fireball at its anchor and RELEASE sends it at the target. Once all three children
 * are gone, caster and target get end notifications and the spell is destroyed.
 */
using UnityEngine;

[AddComponentMenu("")]
public class FlameBroil : SpellEffectRMFX {

	[System.Serializable]
	public class FB_Impacts {

		public NamedEffectRMFX primary;
		public NamedEffectRMFX secondary;
		public NamedEffectRMFX fizzle;
	}

	[System.Serializable]
	public class FB_Parameters {

		public bool planarZodiacs;
		public bool enableFireRing = true;
		public bool projectorZodiacs = true;

		[System.NonSerialized]
		public Vector3 groundNormal;
	}

	[System.Serializable]
	public class FB_ChildEffects {

		public FB_Conjuring conjuringPrefab;
		public FB_FireRing fireRingPrefab;
		public MissileEffectRMFX fireBallPrefab;
		public FB_Impacts impactPrefabs;
		public bool hideChildEffects;
	}

	public FB_Parameters spellParameters;
	public FB_ChildEffects childEffects;
	public RMFXCore.GroundConformData groundConform;

	/// <summary>
	/// Holds the current stage; swapping it is how stages change.
	/// </summary>
	private delegate void UpdateDelegate();
	private UpdateDelegate updateDelegate;

	private EffectResponderImplantRMFX spellCaster;
	private EffectResponderImplantRMFX spellTarget;

	private FB_Conjuring liveConjuringGroup;
	private FB_FireRing liveFireRingGroup;
	private MissileEffectRMFX liveFireBall;

	private Transform castingAnchor;
	private Transform fireBallAnchor;

	/// <summary>
	/// Each flag is set once so ignition and release happen at most one time per spell.
	/// </summary>
	private bool fireBallIgnited;
	private bool fireBallReleased;

	protected override void Start() {

		base.Start();

		spellCaster = ResolveSpellCaster();
		spellTarget = ResolveSpellTarget();

		// A missing caster, target or anchor, already logged by the resolvers, ends the spell at
		// once.
		if ((null == spellCaster) || (null == spellTarget)) {
			Destroy(gameObject);
			return;
		} else if (spellCaster.GetInstanceID() == spellTarget.GetInstanceID()) {
			Debug.LogWarning(GetType().Name + ": Cannot cast, spellCaster and spellTarget are the same. => " + name);
			Destroy(gameObject);
			return;
		} else if (!ParametersAreValid()) {
			Destroy(gameObject);
			return;
		}

		SanitizeParameters();

		spellCaster.OnBeginEffect(effectName, effectTarget, gameObject);

		// Only set when still null, so an OnContinueEffect that came before Start keeps its
		// Preroll stage.
		if (updateDelegate == null) {
			updateDelegate = Update_WaitForContinue;
		}
	}

	/// <summary>
	/// Stages run in LateUpdate and replace base LateUpdate entirely.
	/// </summary>
	protected override void LateUpdate() {

		if (updateDelegate != null) {
			updateDelegate();
		}
	}

	public void OnContinueEffect() {
		updateDelegate = Update_Preroll;
	}

	public override void OnInterruptEffect() {

		if (null != liveConjuringGroup) {
			liveConjuringGroup.BroadcastMessage("OnInterruptEffect", SendMessageOptions.DontRequireReceiver);
		}
		if (null != liveFireRingGroup) {
			liveFireRingGroup.BroadcastMessage("OnInterruptEffect", SendMessageOptions.DontRequireReceiver);
		}
		// A released fireball is left flying; only one still held at the anchor is interrupted.
		if ((null != liveFireBall) && !fireBallReleased) {
			liveFireBall.BroadcastMessage("OnInterruptEffect", SendMessageOptions.DontRequireReceiver);
		}

		Destroy(gameObject);
	}

	private void Update_DoNothing() {

	}

	private void Update_WaitForContinue() {

	}

	/// <summary>
	/// Runs for one frame, then hands over to Update_Active.
	/// </summary>
	private void Update_Preroll() {

		// compute conformal ground normal
		Vector3 conformPos;
		Vector3 groundNormal;
		RMFXCore.ConformToGround(groundConform, castingAnchor.position, out conformPos, out groundNormal);
		// The normal is stored in spellParameters so SetParameters passes it to both groups'
		// zodiacs.
		spellParameters.groundNormal = groundNormal;

		// effect groups
		liveConjuringGroup = Object.Instantiate<FB_Conjuring>(childEffects.conjuringPrefab, castingAnchor.position, castingAnchor.rotation);
		if (null != liveConjuringGroup) {
			liveConjuringGroup.InitEffectGroupInstance(this, "FB Conjuring FX", childEffects.hideChildEffects);
			liveConjuringGroup.SetParameters(spellParameters);
		}

		// The fire ring is optional; a missing prefab was only warned about in ParametersAreValid.
		if (spellParameters.enableFireRing && (null != childEffects.fireRingPrefab)) {
			liveFireRingGroup = Object.Instantiate<FB_FireRing>(childEffects.fireRingPrefab, castingAnchor.position, castingAnchor.rotation);
			if (null != liveFireRingGroup) {
				liveFireRingGroup.InitEffectGroupInstance(this, "FB FireRing FX", childEffects.hideChildEffects);
				liveFireRingGroup.SetParameters(spellParameters);
			}
		}

		updateDelegate = Update_Active;
	}

	private void Update_Active() {

		// Destroy takes effect at frame end, so the checks below still run this frame.
		if ((null == liveConjuringGroup) && (null == liveFireRingGroup) && (null == liveFireBall)) {

			spellCaster.OnEndEffect(effectName, gameObject);
			spellTarget.OnEndEffect(effectName + " Impact", gameObject);
			Destroy(gameObject);
		}

		// Ignition waits for the caster's ACTION event; the missile transform is then handed to
		// the caster.
		if (!fireBallIgnited && (0 != (spellCaster.eventMask & RMFXCore.EventBits.ACTION))) {

			liveFireBall = IgniteFireBall();
			spellCaster.SetMissileTransform(effectName, liveFireBall.transform, gameObject);
		}

		// Until release the fireball is pinned to the anchor each frame.
		if ((null != liveFireBall) && !fireBallReleased) {
			liveFireBall.transform.position = fireBallAnchor.position;
		}

		// Checked after ignition, so ACTION and RELEASE in the same frame ignite and release
		// together.
		if (!fireBallReleased && (0 != (spellCaster.eventMask & RMFXCore.EventBits.RELEASE))) {
			ReleaseFireBall();
		}
	}

	/// <summary>
	/// Besides validation, this fills castingAnchor and fireBallAnchor, which later stages need.
	/// Parameters are modified before anchors are read, and a missing fireball anchor fails the
	/// whole cast.
	/// </summary>
	private EffectResponderImplantRMFX ResolveSpellCaster() {

		EffectResponderImplantRMFX returnValue = null;

		// initialize source
		if (null != effectSource) {
			returnValue = effectSource.GetComponent<EffectResponderImplantRMFX>();
		}

		// validate caster
		if (null == returnValue) {
			Debug.LogWarning(GetType().Name + ": Cannot cast, spellCaster is missing. => " + name);
			return null;
		} else if (!returnValue.IsValidEffectResponder(effectName, effectTarget, gameObject)) {
			Debug.LogWarning(GetType().Name + ": Cannot cast, spellCaster is invalid for this spell. => " + name);
			return null;
		}

		// modify spell parameters
		returnValue.ModifyEffectParameters(effectName, spellParameters);

		// casting anchor; substitute spellCaster transform if missing
		castingAnchor = returnValue.GetConstraintTransform(effectName, "Casting Anchor");
		if (null == castingAnchor) {
			castingAnchor = returnValue.transform;
		}

		// fireball anchor; defined mandatory in this class
		fireBallAnchor = returnValue.GetConstraintTransform(effectName, "FireBall Anchor");
		if (null == fireBallAnchor) {
			Debug.LogWarning(GetType().Name + ": Cannot cast, spellCaster lacks \"FireBall Anchor\" constraint. => " + name);
			return null;
		}

		return returnValue;
	}

	/// <summary>
	/// The target only needs a responder; it is not validated here.
	/// </summary>
	private EffectResponderImplantRMFX ResolveSpellTarget() {

		EffectResponderImplantRMFX returnValue = null;

		// initialize target
		if (null != effectTarget) {
			returnValue = effectTarget.GetComponent<EffectResponderImplantRMFX>();
		}

		// validate target
		if (null == returnValue) {
			Debug.LogWarning(GetType().Name + ": Cannot cast, spellTarget is missing. => " + name);
			return null;
		}

		return returnValue;
	}

	/// <summary>
	/// Missing conjuring or fireball prefabs stop the cast; a missing fire ring prefab only warns.
	/// </summary>
	private bool ParametersAreValid() {

		if (null == childEffects.conjuringPrefab) {
			Debug.LogWarning(GetType().Name + ": Cannot cast, conjuringPrefab is missing. => " + name);
			return false;
		}

		if (spellParameters.enableFireRing && (null == childEffects.fireRingPrefab)) {
			Debug.LogWarning(GetType().Name + ": fireRingPrefab is missing. => " + name);
		}

		if (null == childEffects.fireBallPrefab) {
			Debug.LogWarning(GetType().Name + ": Cannot cast, fireBallPrefab is missing. => " + name);
			return false;
		}

		return true;
	}

	private void SanitizeParameters() {

		// A zero mask means unset and falls back to the walkable layers.
		if (groundConform.raycastLayerMask == 0) {
			groundConform.raycastLayerMask = RMFXCore.GetWalkableLayerMask();
		}
	}

	private MissileEffectRMFX IgniteFireBall() {

		// orb vector
		var abPos = fireBallAnchor.position;
		// Position comes from the fireball anchor but rotation from the caster.
		var abRot = spellCaster.transform.rotation;

		// fire ball
		var returnValue = Object.Instantiate<MissileEffectRMFX>(childEffects.fireBallPrefab, abPos, abRot);
		if (null != returnValue) {

			// hierarchy visibility control
			if (childEffects.hideChildEffects && !RMFXCore.DoNotHideEffects()) {
				returnValue.gameObject.hideFlags |= (HideFlags.HideInHierarchy);
			}

			// explosion data synchronization
			returnValue.effectSource = null;
			returnValue.effectTarget = effectTarget;
			returnValue.missileOwner = gameObject;
			returnValue.impactPrefabs.primary = childEffects.impactPrefabs.primary;
			returnValue.impactPrefabs.secondary = childEffects.impactPrefabs.secondary;
			returnValue.impactPrefabs.fizzle = childEffects.impactPrefabs.fizzle;
		}

		fireBallIgnited = true;

		return returnValue;
	}

	private void ReleaseFireBall() {

		if (null != liveFireBall) {
			liveFireBall.SendMessage("OnMissileEngage", effectTarget, SendMessageOptions.DontRequireReceiver);
		}

		// Set even without a live fireball, so release is not retried.
		fireBallReleased = true;
	}

	public void OnMissileImpact(MissileDriveRMFX.OnImpactParams impactParams) {

		// The "<effectName> Impact" effect begun here is ended in Update_Active once all children
		// are gone.
		if ((null != spellTarget) && spellTarget.IsValidEffectResponder(effectName + " Impact", spellTarget.gameObject, gameObject)) {
			spellTarget.OnBeginEffect(effectName + " Impact", spellTarget.gameObject, gameObject);
		}
	}
}
