/*
 * Casting-side responder for the fireball effect. On begin it disengages the caster's motor,
 * starts a warmup if one is due, and then runs a state machine whose current step LateUpdate
 * calls. Once dramaticPause has passed, the effect is told to continue and four timed callbacks
 * lift the arm, ignite and release the fireball, and lower the arm. When the warmup time is over,
 * control returns to the caster; an interrupt re-engages the motor and parks the state machine.
 */
using UnityEngine;
using System.Collections;

[AddComponentMenu("")]
public class FB_CastingResponder_Constructor : ConstructorResponderBase
{
	/// <summary>
	/// Lift length also sets when the lift starts, so the arm is raised by the time ignition fires
	/// at 1.5 s.
	/// </summary>
	private float armLiftDuration = 0.4f;
	private float armLowerDuration = 0.2f;

	#region Runtime FSM methods

	private delegate void UpdateDelegate();
	private UpdateDelegate updateDelegate;

	// Casting responders need to reference these values to be able to respond to interruptions.
	private EffectResponderImplantRMFX liveSpellCaster;
	private GameObject liveSpellObject;
	
	public float dramaticPause = 0;
	private float startTime;
	private float elapsedTime;
	private float warmupDuration;

	public override void BeginEffectResponse(EffectResponderImplantRMFX implant, GameObject target, GameObject effect)
	{
		// Cache the caster for interruption handling later.
		liveSpellCaster = implant;
		liveSpellObject = effect;

		// Warmup covers the pause plus the spell's casting time; a 0.5 s pause with a 1.0 s
		// casting duration gives 1.5 s.
		warmupDuration = dramaticPause + GetCastingDuration(liveSpellObject);

		// Control.
		liveSpellCaster.DisengageCharacterMotor();

		// Warm up FX
		if (warmupDuration > 0.0f) { liveSpellCaster.BeginWarmupPhase(effectName, liveSpellObject, warmupDuration); }

		// Set state.
		startTime = Time.time;
		updateDelegate = Update_Preroll;
	}

	public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
	{
		switch (constraintName)
		{
			case "FireBall Anchor":		return implant.transform.Find(HierarchyPath.RightHandMount);
			case "Casting Anchor":		return implant.transform.Find(HierarchyPath.BaseAnchor);
			default: 					return null;
		}
	}

	public override void InterruptEffectResponse(EffectResponderImplantRMFX implant)
	{
		if (liveSpellCaster != null)
		{
			liveSpellCaster.EngageCharacterMotor();
		}

		base.InterruptEffectResponse(implant);
		// Set after the base call so LateUpdate stops stepping the interrupted cast.
		updateDelegate = Update_DoNothing;
	}

	#endregion

	#region Runtime Helper Methods

	protected override void Start ()
	{
		// Keeps LateUpdate from calling a null delegate before any effect has begun, without
		// undoing a begin that ran before Start.
		if (updateDelegate == null) { updateDelegate = Update_DoNothing; }
	}

	// Update loop.
	void LateUpdate()
	{
		// Measured from the begin call, so both Preroll and Live compare against the same start
		// time.
		elapsedTime = Time.time - startTime;
		updateDelegate();
	}

	// Exit loop.
	void Update_DoNothing() { }

	void Update_Preroll()
	{
		if (elapsedTime > dramaticPause)
		{
			// Tell RMFX that I am ready to proceed to the next phase.
			liveSpellObject.SendMessage("OnContinueEffect", SendMessageOptions.DontRequireReceiver);
			updateDelegate = Update_Live;

			// Queue event calls.
			Invoke("liftArm_CALLBACK", 1.5f - armLiftDuration);
			Invoke("igniteFireball_CALLBACK", 1.5f);
			Invoke("releaseFireball_CALLBACK", 2.0f);
			// Lowering begins 0.1 s after release.
			Invoke("lowerArm_CALLBACK", 2.1f);
		}
	}

	void Update_Live()
	{
		if (elapsedTime > warmupDuration)
		{
			// Ends the warmup only when one was begun, which happened only for a positive
			// duration.
			if (warmupDuration > 0.0f)
			{
				liveSpellCaster.EndWarmupPhase(effectName, liveSpellObject);
			}

			// Restore control to the spell caster.
			liveSpellCaster.EngageCharacterMotor();
			
			// Go into inactive state.
			updateDelegate = Update_DoNothing;
		}
	}
	
	static float GetCastingDuration(GameObject spellObject)
	{
		SpellEffectRMFX spellEffect = spellObject.GetComponent<SpellEffectRMFX>();
		// A spell object without SpellEffectRMFX counts as having no casting time.
		return (spellEffect != null) ? spellEffect.castingDuration : 0.0f;
	}

	void liftArm_CALLBACK()
	{
		LiftRightArm(liveSpellCaster, armLiftDuration);
	}

	void lowerArm_CALLBACK()
	{
		LowerRightArm(armLowerDuration);
	}

	void igniteFireball_CALLBACK()
	{
		liveSpellCaster.ManufactureActionEvent();
	}

	void releaseFireball_CALLBACK()
	{
		liveSpellCaster.ManufactureReleaseEvent();
	}
	#endregion
}
