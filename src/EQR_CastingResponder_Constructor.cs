using UnityEngine;

[AddComponentMenu("")]
public class EQR_CastingResponder_Constructor : ConstructorResponderBase
{
	#region Runtime FSM methods

	private delegate void UpdateDelegate();
	private UpdateDelegate updateDelegate;

	// Casting responders need to reference these values to be able to respond to interruptions.
	private EffectResponderImplantRMFX liveSpellCaster;
	private GameObject liveSpellObject;
	private float startTime;
	private float elapsedTime;

	public override void BeginEffectResponse(EffectResponderImplantRMFX implant, GameObject target, GameObject effect)
	{
		// Cache the caster for interruption handling later.
		liveSpellCaster = implant;
		// The motor stays disengaged until Update_Active re-engages it.
		liveSpellObject = effect;

		// Control.
		liveSpellCaster.DisengageCharacterMotor();

		// Animation.
		Animation anim = liveSpellCaster.GetComponent<Animation>();
		// A caster without an Animation still runs the control and timing below.
		if (anim != null) { anim.CrossFade(ClipNames.IdleSummoning, 0.25f); }
		
		// Set state.
		startTime = Time.time;
		updateDelegate = Update_Active;
	}

	public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
	{
		if (constraintName == "Casting Anchor")
		{
			return implant.transform.Find(HierarchyPath.BaseAnchor);
		}

		return null;
	}

	#endregion

	#region Runtime Helper Methods
	public float dramaticPause = 0;

	protected override void Start ()
	{
		// BeginEffectResponse may have already set a state before Start runs, so only fill in the
		// idle state when none is set.
		if (updateDelegate == null) { updateDelegate = Update_DoNothing; }
	}

	// Update loop.
	void LateUpdate()
	{
		elapsedTime = Time.time - startTime;
		updateDelegate();
	}

	// Exit loop.
	void Update_DoNothing() { }

	void Update_Active()
	{
		// With dramaticPause at 0, this proceeds on the first LateUpdate where any time has
		// passed.
		if (elapsedTime > dramaticPause)
		{
			// Restore control to the spell caster.
			liveSpellCaster.EngageCharacterMotor();

			// Tell RMFX that I am ready to proceed to the next phase.
			liveSpellObject.SendMessage("OnContinueEffect", SendMessageOptions.DontRequireReceiver);

			// Go into inactive state.
			updateDelegate = Update_DoNothing;
		}
	}

	#endregion
}
